/*
 * Holds the rule modifiers for one run and builds them from a list of JSON-style dictionaries.
 * ReadGameChanges switches on each entry's "type" key and stores the entry as a scalar multiplier,
 * a flag, a list, or one of the nested rule objects declared below. A later entry of the same
 * scalar type overwrites an earlier one, while list-based types accumulate. Rules that need live
 * hooks during play also go into activeGameChanges, which InitActive, AreaChanged and Clear walk
 * with the controller. Many nested rules derive from ChangeByArea, which keeps its entries sorted
 * by minimum area and picks the one for the current area level, optionally folding high levels
 * back into a loop.
 */
using System.Collections.Generic;
using System;
using MiniJSON;
using Engine.Utilities;
using CrusadersGame.Defs;
using Engine.Display;
using CrusadersGame.GameScreen;
using UnityEngine;
using CrusadersGame.FormationAbilities;
using CrusadersGame.Effects;
using Extensions = Engine.Utilities.Extensions;
using System.Linq;

namespace CrusadersGame.GameChanges {
	public class GameRules {
		double treasureMonsterOdds = .01; //Range of 0-1
		bool dontShowObjective = false; //Does not display quest data
		

		/// <summary>
		/// Read from the "x" key of a change_wipe_point rule and exposed through WipePoint. It
		/// stays 0 until such a rule or the setter changes it.
		/// </summary>
		int changeWipePoint = 0;

		/// <summary>
		/// Running sum of every Chance added to randomMonsters. GetRandomMonster rolls against it,
		/// so a total of 0 means no random monster is ever returned.
		/// </summary>
		double randomMonsterChanceTotal = 0;
		
		/// <summary>
		/// Scales questKillGoalBase in QuestKillGoal. It is set by quest_requirement_multiplier
		/// rules or by the public setter.
		/// </summary>
		double questRequirementMultiplier = 1;
		public bool IsQAOnly { get { return dontShowObjective; } }
		public double TreasureMonsterOdds { get { return treasureMonsterOdds; } }
		public double QuestRequirementMultiplier { get { return questRequirementMultiplier; } set { questRequirementMultiplier = value; } }
		int questKillGoalBase = 25;
		/// <summary>
		/// Rounds base times multiplier with Math.Round's default to-even mode, then raises the
		/// result to at least 1. Multiplier 0.5 gives 12.5, which rounds to 12. Multiplier 0.01
		/// gives 0.25, which rounds to 0 and is raised to 1.
		/// </summary>
		public int QuestKillGoal { get { return Math.Max(1, (int)Math.Round(questKillGoalBase * questRequirementMultiplier)); } }

		double enemyMultiplier = 1;
		public double EnemyMultiplier { get { return enemyMultiplier; } set { enemyMultiplier = value; } }

		public int WipePoint { get { return changeWipePoint; } set { changeWipePoint = value; } }
		double spawnSpeedMultiplier = 1;
		public double SpawnSpeedMultiplier { get { return spawnSpeedMultiplier; } set { spawnSpeedMultiplier = value; } }
		/// <summary>
		/// Candidates for GetRandomMonster, kept in insertion order. That order decides which slice
		/// of the roll each entry owns.
		/// </summary>
		List<RandomMonsterInfoBase> randomMonsters = new List<RandomMonsterInfoBase>();

		/// <summary>
		/// Keys from cant_use_buff_effect rules. Because this is a set, a repeated key is stored
		/// once.
		/// </summary>
		HashSet<string> cantUseBuffEffect = new HashSet<string>();
		public HashSet<string> DisabledBuffEffects { get { return cantUseBuffEffect; } }
		HashSet<string> cantUseEffects = new HashSet<string>();
		public HashSet<string> DisabledEffects { get { return cantUseEffects; } }

		/// <summary>
		/// Null means no limit was set. A limit_active_crusaders rule sets it from "max".
		/// </summary>
		int? limitActiveCrusaders;
		public int? MaxActiveCrusaders { get { return limitActiveCrusaders; } }
		/// <summary>
		/// Tag string from the "by_tags" of a disallow_crusaders rule, stored as written.
		/// </summary>
		string disallowCrusaders;
		public string DisallowCrusaderTags { get { return disallowCrusaders; } }
		/// <summary>
		/// Built from only_allow_crusaders or only_allow_crusaders_by_area. A second such rule
		/// replaces the first entirely.
		/// </summary>
		public OnlyAllowCrusadersInfo OnlyAllowCrusaders;

		double monsterMoveSpeedMultiplier = 1;
		public double MonsterMoveSpeedMultiplier { get { return monsterMoveSpeedMultiplier; } set { monsterMoveSpeedMultiplier = value; } }

		/// <summary>
		/// Stays null until a disallow_crusaders rule supplies "by_ids".
		/// </summary>
		List<int> disallowCrusaderIds;
		public List<int> DisallowCrusaderIds { get { return disallowCrusaderIds; } }

		AreaHeroesBlocked heroesBlockedByArea;
		public AreaHeroesBlocked HeroesBlockedByArea { get { return heroesBlockedByArea; } }

		FormationDef formation;
		/// <summary>
		/// Fallback layout parsed by the constructor: ten slots, each with screen coordinates, a
		/// column index and adjacency given as indexes into the same array. A "formation" rule
		/// replaces the parsed result.
		/// </summary>
		string defaultFormationJSON = "{\"type\":\"formation\",\"name\":\"Default Formation\",\"formation\":[{\"x\": 381, \"y\": 160, \"col\": 0, \"adj\":[1, 2]},{\"x\":275, \"y\":120, \"col\":1, \"adj\":[0,2,3,4]},{\"x\":275, \"y\":200, \"col\":1, \"adj\":[0,1,4,5]},{\"x\":169, \"y\":80, \"col\":2, \"adj\":[1,4,6,7]},{\"x\":169, \"y\":160, \"col\":2, \"adj\":[1,2,3,5,7,8]},{\"x\":169, \"y\":240, \"col\":2, \"adj\":[2,4,8,9]},{\"x\":63, \"y\":40, \"col\":3, \"adj\":[3,7]},{\"x\":63, \"y\":120, \"col\":3, \"adj\":[3,4,6,8]},{\"x\":63, \"y\":200, \"col\":3, \"adj\":[4,5,7,9]},{\"x\":63, \"y\":280, \"col\":3, \"adj\":[5,8]}]}";
		public FormationDef Formation { get { return formation; } }

		/// <summary>
		/// Returned as is by InitialFormation. An initial_formation rule swaps in the list read
		/// from "initial".
		/// </summary>
		List<int> initial_formation = new List<int> { -1, -1, -1, -1, -1, -1, -1, -1, 1, -1, -1, -1 };
		public List<int> InitialFormation { get { return initial_formation; } }
		
		DifficultyAdjustmentData difficultyAdjustment = new DifficultyAdjustmentData();
		public DifficultyAdjustmentData DifficultyAdjustment { get { return difficultyAdjustment; } }

		/// <summary>
		/// Set from "mult" or "divisor" of gold_adjustment rules; the case in ReadGameChanges
		/// decides which one wins.
		/// </summary>
		double monsterGoldMultiplier = 1;
		public double MonsterGoldMultiplier { get { return monsterGoldMultiplier; } }

		/// <summary>
		/// Both upgrade lists only grow. Single and plural enable and disable rules append to them,
		/// so an ID may appear more than once.
		/// </summary>
		List<int> enabledUpgrades = new List<int>();
		public List<int> EnabledUpgrades { get { return enabledUpgrades; } }
		List<int> disabledUpgrades = new List<int>();
		public List<int> DisabledUpgrades { get { return disabledUpgrades; } }

		double monsterHealthAdjustment = 1;
		public double MonsterHealthMultiplier { get { return monsterHealthAdjustment; } }
		double crusaderCostAdjustment = 1;
		public double CrusaderCostMultiplier { get { return crusaderCostAdjustment; } }

		bool noAbandon = false;
		public bool NoAbandon { get { return noAbandon; } }

		public SlotOffsetSet SlotOffsets = new SlotOffsetSet();

		public SlotEffects SlotEffectsByArea;

		ChangeByArea<EscortInfo> escorts = new ChangeByArea<EscortInfo>();
		public ChangeByArea<EscortInfo> Escorts { get { return escorts; } }

		/// <summary>
		/// Set to true by an unknown_formation_changes rule. Nothing in this class sets it back to
		/// false.
		/// </summary>
		bool unknownFormationChanges = false;
		public bool UnknownFormationChanges { get { return unknownFormationChanges; } }

		ChangeByArea<GameRules.HeroDeathWipeData> heroDeathWipes = new ChangeByArea<GameRules.HeroDeathWipeData>();
		public ChangeByArea<GameRules.HeroDeathWipeData> HeroDeathWipes { get { return heroDeathWipes; } }

		BossDropBuffData bossDropsBuff;
		public BossDropBuffData BossDropsBuff{ get { return bossDropsBuff; } }

		MonsterDropBuffData monsterDropsBuff;
		public MonsterDropBuffData MonsterDropsBuff { get { return monsterDropsBuff; }  }

		/// <summary>
		/// Null unless a replace_all_bosses rule supplies a monster ID.
		/// </summary>
		int? replaceAllBosses;
		public int? ReplaceAllBossesWithMonsterID { get { return replaceAllBosses; } }

		double crusaderDPSAdjustment = 1;
		public double CrusaderDPSMultiplier { get { return crusaderDPSAdjustment; } }

		bool noIdolBonuses = false;
		public bool NoIdolBonuses { get { return noIdolBonuses; } }

		bool noTalentBonuses = false;
		public bool NoTalentBonuses { get { return noTalentBonuses; } }

		//Monster ID to the effect data
		public Dictionary<int, MonsterEffectsInfo> MonsterEffects = new Dictionary<int,MonsterEffectsInfo>();

		public SlotDOT SlotDOT;

		public Engine.Utilities.RefPair<string, string> MustMatchTags;

		public SlotFormationAbilities AddedSlotFormationAbilities;

		public double MonsterDamageModifier = 1;
		/// <summary>
		/// Starts true; only a no_offline_gold rule clears it.
		/// </summary>
		public bool AllowOfflineGold = true;

		/// <summary>
		/// Each override list stays null unless its own key appears in a replace_all_enemies rule.
		/// A rule with only monster_ids leaves the boss and treasure lists untouched.
		/// </summary>
		public List<int> OverrideMonsterIDs;
		public List<int> OverrideBossIDs;
		public List<int> OverrideTreasureMonsterIDs;

		public SeatFormationAbilitiesByArea AddedSeatFormationAbilities;

		/// <summary>
		/// GetRulesArea consults these in the order the rules were read.
		/// </summary>
		public List<ChangeAreaQuest> ChangeAreaQuests = new List<ChangeAreaQuest>();

		public RandomCrusaderDamage RandomCrusaderDamage;

		/// <summary>
		/// Properties come from add_monster_properties. AddedMonsterPropertiesIgnoreIDs is null
		/// when that rule has no ignore_monster_ids.
		/// </summary>
		public Dictionary<string, object> AddedMonsterProperties;
		public HashSet<int> AddedMonsterPropertiesIgnoreIDs;
		public bool AddMonsterPropertiesToBossAreas = false;

		public GoldBonusAdjustment GoldBonusAdjustmentChange;

		/// <summary>
		/// Accumulates every effect_strength_by_area rule; each one is also placed in
		/// activeGameChanges.
		/// </summary>
		List<EffectStrengthByArea> EffectStrengthByAreaChanges = new List<EffectStrengthByArea>();

		List<GlobalEffectStacks> GlobalEffectStacksChanges = new List<GlobalEffectStacks>();

		public DarkenByArea DarkenByAreaChange;

		public FrightMonsters FrightMonsters;
		public BloodGlobDebuffs BloodGlobDebuffs;

		public TimedEffects TimedEffects;

		public RandomEffectTween RandomEffectTween;

		public KilledMonstersStackEffect KilledMonstersStackEffect;

		/// <summary>
		/// Both stay null unless their rule type is read, and null means the rule is off.
		/// </summary>
		public double? XPDecreasesDPSAtRate = null;
		public int? FixedXPMinutes = null;

		public MovingEffects MovingEffects;
		public SpreadingEffects SpreadingEffects;
		public DamageFromKilledMonsters DamageFromKilledMonsters;

		public ReduceCrusaderLevelsByAreaInfo ReduceCrusaderLevelsByArea;

		public RandomMonsterWaveInfo RandomMonsterWaves;

		/// <summary>
		/// Read from an auto_gold_pickup_multiplier rule. The icon ID keeps its default unless
		/// gold_graphic_id is given.
		/// </summary>
		public double AutomaticallyPickedUpGoldMultiplier = 1;

		public int AutoGoldDebuffIconID = 4403;

		/// <summary>
		/// Set from the "amount" of a steal_quest_goobers rule. The slot list stays null when
		/// slot_ids is absent.
		/// </summary>
		public double? StolenQuestGooberChance = null;
		public List<int> StolenQuestGooberSlots = null;

		/// <summary>
		/// Parses the default formation for each new instance and names it from a text define. Any
		/// exception from parsing, from FormationDef or from the text lookup is caught and logged.
		/// Depending on where it failed, formation is left null or left unnamed until a formation
		/// rule replaces it.
		/// </summary>
		public GameRules() {
			Dictionary<string, object> defaultJsonObj = null;
			try {
				defaultJsonObj = Json.Deserialize(defaultFormationJSON) as Dictionary<string, object>;
				formation = new FormationDef(defaultJsonObj);
				formation.Name = CrusadersGameDataSet.Instance.GetTextDefineByKey("default_formation_name");
			} catch {
				Debug.Log("error default formation json! WTF?");
			}
		}

		/// <summary>
		/// Returns the replacement from the first ChangeAreaQuest, in reading order, that applies
		/// to this level and area. Later matches are never consulted. With no match, the passed def
		/// comes back unchanged.
		/// </summary>
		public CrusadersGame.Defs.AreaDef GetRulesArea(int level, int area, CrusadersGame.Defs.AreaDef def) {
			foreach (ChangeAreaQuest changeArea in ChangeAreaQuests) {
				if (changeArea.AppliesToArea(level, area, def)) {
					return changeArea.GetAreaDefReplacement(area, def);
				}
			}
			return def;
		}

		/// <summary>
		/// Adds one random_monster rule to the pool. It grows randomMonsterChanceTotal by exactly
		/// the chance it adds, so the roll in GetRandomMonster stays aligned with the entries.
		/// </summary>
		public void AddRandomMonsters(Dictionary<string, object> details) {
			bool powerBoosts = details.ContainsKey("power_boosts") && SafeRead.Bool(details, "power_boosts");
			bool indestructible = details.ContainsKey("indestructible") && SafeRead.Bool(details, "indestructible");
			bool blocksSpawns = !details.ContainsKey("blocks_spawns") || SafeRead.Bool(details, "blocks_spawns");
			double chance = SafeRead.Double(details, "chance");
			// A future-boss entry needs a two-element range. Any other length adds nothing and
			// leaves the chance total unchanged.
			if (details.ContainsKey("use_random_future_boss_def")) {
				var range = SafeRead.ListInt(details, "use_random_future_boss_def");
				if (range.Count == 2) {
					RandomMonsterInfoBase futureMonsterInfo = new FutureBossRandomMonsterInfo(chance, details) {
						MinRange = range[0],
						MaxRange = range[1]
					};
					randomMonsters.Add(futureMonsterInfo);
					this.randomMonsterChanceTotal += chance;
				}
			} else {
				List<int> monsterIds;
				// monster_ids wins over monster_id. With neither key the list is empty and the
				// rule adds nothing.
				if (details.ContainsKey("monster_ids")) {
					monsterIds = SafeRead.ListInt(details, "monster_ids");
				} else {
					monsterIds = new List<int>();
					if (details.ContainsKey("monster_id")) {
						monsterIds.Add(SafeRead.Int(details, "monster_id"));
					}
				}
				if (monsterIds.Count > 0) {
					// The rule's chance is split evenly: chance 0.3 over three IDs gives 0.1 per
					// monster, so the rule still adds 0.3 to the total.
					double chancePerMonsterForThis = chance / monsterIds.Count;
					foreach (var monsterID in monsterIds) {
						// Each entry gets its own copy of the monster definition from the data
						// set.
						MonsterDef def = CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterID).Copy();

						RandomMonsterInfoBase monsterInfo = new RandomMonsterInfo(chancePerMonsterForThis, details) {
							Def = def
						};
						randomMonsters.Add(monsterInfo);
						this.randomMonsterChanceTotal += chancePerMonsterForThis;
					}
				}
			}
		}
		/// <summary>
		/// Rolls once and walks the entries as consecutive slices of the chance total. With chances
		/// 0.1 and 0.2 the total is 0.3. A roll of 0.15 fails the first test (0.15 &lt;= 0.1),
		/// moves lastPartial to 0.1, then passes the second (0.15 &lt;= 0.3) and returns the second
		/// entry. A roll at or above 0.3 skips the loop and returns null, meaning no random monster
		/// this time.
		/// </summary>
		public RandomMonsterInfoBase GetRandomMonster() {
			double rand = Engine.Utilities.Utils.RandomDouble();
			if (rand < this.randomMonsterChanceTotal) {
				double lastPartial = 0;
				foreach (var randInfo in randomMonsters) {
					if (rand <= lastPartial + randInfo.Chance) {
						return randInfo;
					} else {
						lastPartial += randInfo.Chance;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Calls RemoveEffects on each active change, then forgets them all. Scalar rules, lists
		/// and rule fields keep their values, so this only tears down live hooks.
		/// </summary>
		public void Clear() {
			foreach (IActiveGameChange activeGameChange in activeGameChanges) {
				activeGameChange.RemoveEffects();
			}
			this.activeGameChanges.Clear();
		}

		/// <summary>
		/// Passes each active change, with the controller, to the shared helper. Nothing is added
		/// to or removed from the set here.
		/// </summary>
		public void InitActive(CrusadersGameController controller) {
			foreach (IActiveGameChange activeGameChange in activeGameChanges) {
				IActiveGameChangeHelpers.InitializeEffects(activeGameChange, controller);
			}
		}
		/// <summary>
		/// Forwards a new area level to each active change through the same helper. HashSet
		/// iteration order is unspecified, so active changes should not rely on running in any
		/// order relative to each other.
		/// </summary>
		public void AreaChanged(int areaLevel, CrusadersGameController controller) {
			foreach (IActiveGameChange activeGameChange in activeGameChanges) {
				IActiveGameChangeHelpers.AreaChanged(activeGameChange, areaLevel, controller);
			}
		}

		/// <summary>
		/// Rule objects that need live hooks during play. Only ReadGameChanges fills it and only
		/// Clear empties it. Because it holds objects, a second rule of the same type adds a second
		/// object while the named field keeps only the latest one.
		/// </summary>
		HashSet<IActiveGameChange> activeGameChanges = new HashSet<IActiveGameChange>();

		/// <summary>
		/// Applies rule entries in list order. Entries without a "type" key, or with a type not
		/// listed below, are skipped silently. sourceName is used only by slot effects rules.
		/// Calling this again adds to the existing state instead of starting over: scalar values
		/// are overwritten, while lists, sets and activeGameChanges keep growing.
		/// </summary>
		public void ReadGameChanges(List<Dictionary<string, object>> ruleChanges, string sourceName) {
			for (int i = 0; i < ruleChanges.Count; i++) {
				var change = ruleChanges[i];
				if (change.ContainsKey("type")) {
					string type = SafeRead.GetString(change, "type");
					switch (type) {
						case "quest_requirement_multiplier":
							QuestRequirementMultiplier = SafeRead.Double(change, "value");
							break;
						case "enemy_multiplier":
							EnemyMultiplier = SafeRead.Double(change, "value");
							break;
						case "change_wipe_point":
							WipePoint = SafeRead.Int(change, "x");
							break;
						case "random_monster":
							AddRandomMonsters(change);
							break;
						case "cant_use_buff_effect":
							cantUseBuffEffect.Add(SafeRead.GetString(change, "buff_effect"));
							break;
						case "cant_use_effect":
							cantUseEffects.Add(SafeRead.GetString(change, "effect_key"));
							break;
						case "limit_active_crusaders":
							limitActiveCrusaders = SafeRead.Int(change, "max");
							break;
						case "only_allow_crusaders_by_area":
						case "only_allow_crusaders":
							OnlyAllowCrusaders = new OnlyAllowCrusadersInfo(type, change);
							break;
						case "disallow_crusaders":
							// Each key is optional. A disallow_crusaders rule with only by_ids
							// leaves an earlier tag string in place.
							if (change.ContainsKey("by_tags")) {
								disallowCrusaders = SafeRead.GetString(change, "by_tags");
							}
							if (change.ContainsKey("by_ids")) {
								disallowCrusaderIds = SafeRead.ListInt(change, "by_ids");
							}
							break;
						case "monster_move_speed_multiplier":
							monsterMoveSpeedMultiplier = SafeRead.Double(change, "value");
							break;
						case "sleep_heroes_by_area":
							heroesBlockedByArea = new AreaHeroesBlocked(change);
							break;
						case "formation":
							formation = new FormationDef(change);
							break;
						case "difficulty_adjustment":
							difficultyAdjustment.ReadFrom(change);
							break;
						case "gold_adjustment":
							// divisor is read after mult, so when both keys are present the
							// divisor decides: divisor 4 gives 1/4 = 0.25 whatever mult says.
							if (change.ContainsKey("mult")) {
								monsterGoldMultiplier = SafeRead.Double(change, "mult");
							}
							if (change.ContainsKey("divisor")) {
								monsterGoldMultiplier = 1d / SafeRead.Double(change, "divisor");
							}
							break;
						case "enable_upgrade":
							enabledUpgrades.Add(SafeRead.Int(change, "upgrade_id"));
							break;
						case "enable_upgrades":
							enabledUpgrades.AddRange(SafeRead.ListInt(change, "upgrade_ids"));
							break;
						case "disable_upgrade":
							disabledUpgrades.Add(SafeRead.Int(change, "upgrade_id"));
							break;
						case "disable_upgrades":
							disabledUpgrades.AddRange(SafeRead.ListInt(change, "upgrade_ids"));
							break;
						case "monster_health_adjustment":
							monsterHealthAdjustment = SafeRead.Double(change, "mult");
							break;
						case "crusader_cost_adjustment":
							crusaderCostAdjustment = SafeRead.Double(change, "mult");
							break;
						case "no_abandon":
							noAbandon = true;
							break;
						case "slot_escort":
							escorts.AddChange(new EscortInfo(change));
							break;
						case "slot_escort_by_area":
							// The by-area form adds one EscortInfo per element of escorts and may
							// set a loop point. The plain form adds a single entry and leaves Loop
							// as it was.
							var escortsInfo = SafeRead.ListDictStrObj(change, "escorts");
							escorts.AddChanges(escortsInfo.Select((dict) => new EscortInfo(dict)));
							escorts.ReadLoopAt(change);
							break;
						case "slot_offset":
							SlotOffsets.AddData(change);
							break;
						case "slot_offset_by_area":
							// Each offset entry goes through SlotOffsetSet.AddData. Entries with
							// min_area become their own change, and entries without it merge into
							// the shared global one.
							SlotOffsets.ReadLoopAt(change);
							var escortAreas = SafeRead.ListDictStrObj(change, "offsets");
							foreach (var offset in escortAreas) {
								SlotOffsets.AddData(offset);
							}
							break;
						case "unknown_formation_changes":
							unknownFormationChanges = true;
							break;
						case "hero_death_wipes":
							heroDeathWipes.AddChange(new HeroDeathWipeData(change));
							break;
						case "hero_death_wipes_by_area":
							heroDeathWipes.ReadLoopAt(change);
							heroDeathWipes.AddChanges(
								SafeRead.ListDictStrObj(change, "wipes").Select(
								(data) => new HeroDeathWipeData(data))
								);
							break;
						case "boss_drops_buff":
							bossDropsBuff = new BossDropBuffData(change);
							break;
						case "monster_drops_buff":
							monsterDropsBuff = new MonsterDropBuffData(change);
							break;
						case "replace_all_bosses":
							replaceAllBosses = SafeRead.Int(change, "monster_id");
							break;
						case "crusader_dps_adjustment":
							crusaderDPSAdjustment = SafeRead.Double(change, "mult");
							break;
						case "no_idol_bonuses":
							noIdolBonuses = true;
							break;
						case "no_talent_bonuses":
							noTalentBonuses = true;
							break;
						case "initial_formation":
							initial_formation = SafeRead.ListInt(change, "initial");
							break;
						case "dont_show_objective":
							dontShowObjective = true;
							break;
						case "slot_effects":
						case "slot_effects_by_area":
							// Kept both as a field and as an active change. sourceName is passed
							// through to the slot effects.
							SlotEffectsByArea = new SlotEffects(change, sourceName);
							activeGameChanges.Add(SlotEffectsByArea);
							break;
						case "monster_has_effects":
							{
								// One MonsterEffectsInfo is shared by all of its monster IDs. If a
								// monster ID already has effects from an earlier rule,
								// Dictionary.Add throws and the remaining entries are not read.
								var effectInfo = new MonsterEffectsInfo(change);
								foreach (int monsterID in effectInfo.MonsterIDs) {
									MonsterEffects.Add(monsterID, effectInfo);
								}
							}
							break;
						case "damage_crusaders_over_time":
							SlotDOT = new SlotDOT(change);
							activeGameChanges.Add(SlotDOT);
							break;
						case "slot_formation_abilites":
							this.AddedSlotFormationAbilities = new SlotFormationAbilities(change);
							break;
						case "monster_damage_adjustment":
							MonsterDamageModifier = SafeRead.Double(change, "mult");
							break;
						case "replace_all_enemies":
							if (change.ContainsKey("monster_ids")) {
								OverrideMonsterIDs = SafeRead.ListInt(change, "monster_ids");
							}
							if (change.ContainsKey("boss_ids")) {
								OverrideBossIDs = SafeRead.ListInt(change, "boss_ids");
							}
							if (change.ContainsKey("treasure_chest_ids")) {
								OverrideTreasureMonsterIDs = SafeRead.ListInt(change, "treasure_chest_ids");
							}
							break;
						case "no_offline_gold":
							AllowOfflineGold = false;
							break;
						case "hero_formation_abilities_by_area":
							this.AddedSeatFormationAbilities = new SeatFormationAbilitiesByArea(change);
							break;
						case "change_area_quest":
							ChangeAreaQuests.Add(new ChangeAreaQuest(change));
							break;
						case "random_crusader_damage":
							this.RandomCrusaderDamage = new RandomCrusaderDamage(change);
							activeGameChanges.Add(this.RandomCrusaderDamage);
							break;
						case "add_monster_properties":
							this.AddedMonsterProperties = SafeRead.DictStrObj(change, "properties");
							// Ignore IDs become a set for lookups, or null when none are given.
							// affects_bosses defaults to false.
							this.AddedMonsterPropertiesIgnoreIDs = change.ContainsKey("ignore_monster_ids") ? new HashSet<int>(SafeRead.ListInt(change, "ignore_monster_ids")) : null;
							this.AddMonsterPropertiesToBossAreas = change.ContainsKey("affects_bosses") && SafeRead.Bool(change, "affects_bosses");
							break;
						case "gold_bonus_adjustment":
							this.GoldBonusAdjustmentChange = new GoldBonusAdjustment(change);
							break;
						case "effect_strength_by_area":
							var egba = new EffectStrengthByArea(change);
							EffectStrengthByAreaChanges.Add(egba);
							activeGameChanges.Add(egba);
							break;
						case "global_effect_stacks":
							GlobalEffectStacks ges = new GlobalEffectStacks(change);
							GlobalEffectStacksChanges.Add(ges);
							activeGameChanges.Add(ges);
							break;
						case "darken_by_area":
							// Both darken rules replace DarkenByAreaChange. darken_area uses the
							// fixed values from InitStatic, while darken_by_area reads its own.
							DarkenByAreaChange = new DarkenByArea();
							DarkenByAreaChange.InitByArea(change);
							activeGameChanges.Add(DarkenByAreaChange);
							break;
						case "darken_area":
							DarkenByAreaChange = new DarkenByArea();
							DarkenByAreaChange.InitStatic(change);
							activeGameChanges.Add(DarkenByAreaChange);
							break;
						case "fright_from_killed_monsters":
							FrightMonsters = new FrightMonsters(change);
							activeGameChanges.Add(FrightMonsters);
							break;
						case "blood_glob_debuff":
							// The effect dictionary and the monster ID are read separately from
							// the rule and passed to the constructor as two arguments.
							BloodGlobDebuffs = new BloodGlobDebuffs(SafeRead.DictStrObj(change, "effect"), SafeRead.Int(change, "monster_id"));
							activeGameChanges.Add(BloodGlobDebuffs);
							break;
						case "timed_effects":
							TimedEffects = new TimedEffects(change);
							activeGameChanges.Add(TimedEffects);
							break;
						case "random_effect_tween":
							RandomEffectTween = new RandomEffectTween(change);
							activeGameChanges.Add(RandomEffectTween);
							break;
						case "killed_monsters_stack_effect":
							KilledMonstersStackEffect = new KilledMonstersStackEffect(change);
							activeGameChanges.Add(KilledMonstersStackEffect);
							break;
						case "xp_decreases_dps":
							XPDecreasesDPSAtRate = SafeRead.Double(change, "rate");
							break;
						case "fixed_xp_rate":
							FixedXPMinutes = SafeRead.Int(change, "minutes");
							break;
						case "spawn_speed_multiplier":
							SpawnSpeedMultiplier = SafeRead.Double(change, "value");
							break;
						case "moving_effects":
							MovingEffects = new MovingEffects(change);
							activeGameChanges.Add(MovingEffects);
							break;
						case "spreading_effects":
							SpreadingEffects = new SpreadingEffects(change);
							activeGameChanges.Add(SpreadingEffects);
							break;
						case "damage_from_killed_monsters":
							DamageFromKilledMonsters = new DamageFromKilledMonsters(change);
							activeGameChanges.Add(DamageFromKilledMonsters);
							break;
						case "even_number_of_tags":
							MustMatchTags = new Engine.Utilities.RefPair<string, string>(SafeRead.GetString(change, "tag1"), SafeRead.GetString(change, "tag2"));
							break;
						case "reduce_crusader_levels_by_area":
							ReduceCrusaderLevelsByArea = new ReduceCrusaderLevelsByAreaInfo(change);
							break;
						case "random_monster_waves":
							// Receives this GameRules, so wave sizes read EnemyMultiplier when a
							// wave is built, not when the rule is read.
							RandomMonsterWaves = new RandomMonsterWaveInfo(this, change);
							break;
						case "auto_gold_pickup_multiplier":
							// mult is read unconditionally. AutoGoldDebuffIconID keeps its default
							// unless gold_graphic_id is present.
							AutomaticallyPickedUpGoldMultiplier = SafeRead.Double(change, "mult");
							if (change.ContainsKey("gold_graphic_id")) {
								AutoGoldDebuffIconID = SafeRead.Int(change, "gold_graphic_id");
							}
							break;
						case "steal_quest_goobers":
							StolenQuestGooberChance = SafeRead.Double(change, "amount");
							if (change.ContainsKey("slot_ids")) {
								StolenQuestGooberSlots = SafeRead.ListInt(change, "slot_ids");
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Base for entries of a ChangeByArea. Ordering compares MinArea with null treated as
		/// 99999, so an entry without a minimum sorts after every entry with a smaller minimum. The
		/// result is the plain difference of the two values.
		/// </summary>
		public class MinAreaChange : IComparable<MinAreaChange>, IComparable {

            public int? MinArea;

            public int CompareTo(MinAreaChange other) {
                return (this.MinArea ?? 99999) - (other.MinArea ?? 99999);
            }

            /// <summary>
            /// The non-generic comparison falls back to the generic one, and any other object
            /// compares as equal.
            /// </summary>
            public int CompareTo(object obj) {
                if (obj is MinAreaChange) {
                    return this.CompareTo((MinAreaChange)obj);
                } else {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Keeps entries in a C5 sorted array ordered by MinArea and tracks which entry applies to
        /// the last area level seen. Callers move to a level with SetNewAreaAndCheckForChange or
        /// UpdateAndGetCurrentChange and read the result from CurrentChange. Before the first such
        /// call, CurrentChange is null.
        /// </summary>
        public class ChangeByArea<T> : IChangeByArea where T : MinAreaChange {
            private C5.SortedArray<T> items = new C5.SortedArray<T>();

            /// <summary>
            /// Index into items of the applying entry, or null when none applies.
            /// </summary>
            private int? lastIndex;
            public T CurrentChange { get { return lastIndex == null ? null : items[(int)lastIndex]; } }

            /// <summary>
            /// Last level after loop mapping. It lets repeated calls for the same level return
            /// early.
            /// </summary>
            private int? lastAreaLevel;

            /// <summary>
            /// Null unless ReadLoopAt found loop_at. When set, levels at or past LoopAt are folded
            /// back into the loop.
            /// </summary>
            public LoopInfo Loop;
            public class LoopInfo {
                public int LoopAt;
                public int LoopStartsAt;
            }

            public T UpdateAndGetCurrentChange(int areaLevel) {
                SetNewAreaAndCheckForChange(areaLevel);
                return this.CurrentChange;
            }
            /// <summary>
            /// loop_starts_at defaults to 1. Without loop_at, Loop keeps whatever value it had.
            /// </summary>
            public void ReadLoopAt(Dictionary<string, object> details) {
                if (details.ContainsKey("loop_at")) {
                    int loopAt = SafeRead.Int(details, "loop_at");
                    int loopStartsAt = 1;
                    if (details.ContainsKey("loop_starts_at")) {
                        loopStartsAt = SafeRead.Int(details, "loop_starts_at");
                    }
                    Loop = new LoopInfo() { LoopAt = loopAt, LoopStartsAt = loopStartsAt };
                }
            }

            /// <summary>
            /// Returns true only when the applying entry changes. A level equal to the last one,
            /// after loop mapping, returns false without rescanning. Entries added after a call are
            /// therefore not seen until a different level is passed.
            /// </summary>
            public bool SetNewAreaAndCheckForChange(int areaLevel) {
                if(Loop != null && areaLevel >= Loop.LoopAt) {
                    // Maps a level past LoopAt back into the loop. With LoopAt 51 and LoopStartsAt
                    // 1, level 51 becomes (50 % 50) + 1 = 1 and level 75 becomes (74 % 50) + 1 =
                    // 25. A LoopAt equal to LoopStartsAt divides by zero.
                    areaLevel = (areaLevel - Loop.LoopStartsAt) % (Loop.LoopAt - Loop.LoopStartsAt);
                    areaLevel += Loop.LoopStartsAt;
                }
                if (lastAreaLevel != null && (int)lastAreaLevel == areaLevel) {
                    return false;
                }
                lastAreaLevel = areaLevel;
                int? foundIndex = null;
                // Scans from the highest position down and takes the first entry with no minimum,
                // or with a minimum at or below the level. Null minimums sort last, so such an
                // entry is found first and applies at every level. With minimums 1, 10 and 20,
                // level 15 stops at the entry with 10. Level 0 finds none and leaves foundIndex
                // null.
                for (int i = items.Count - 1; i >= 0; i--) {
                    int? min = items[i].MinArea;
                    if(min == null || (min != null && (int)min <= areaLevel)) {
                        foundIndex = i;
                        break;
                    }
                }
                // True when the index differs, or when one side is null and the other is not. The
                // second test is needed because the first maps null to 0, so null versus index 0
                // would otherwise look unchanged.
                var result = (foundIndex ?? 0) != (lastIndex ?? 0) || (foundIndex == null) != (lastIndex == null);
                lastIndex = foundIndex;
                return result;
            }

            /// <summary>
            /// Returns the live sorted array itself, so changes made through it affect later scans.
            /// </summary>
            public C5.SortedArray<T> GetAll() { return items;  }
            /// <summary>
            /// Adding entries does not reset lastAreaLevel or lastIndex; see
            /// SetNewAreaAndCheckForChange.
            /// </summary>
            public void AddChange(T change) {
                items.Add(change);
            }
            public void AddChanges(IEnumerable<T> changes) {
                items.AddRange(changes);
            }
        }

        public interface IChangeByArea {
            bool SetNewAreaAndCheckForChange(int areaLevel);
        }

        /// <summary>
        /// One area entry of an OnlyAllowCrusadersInfo. It stores only an index and reads tags and
        /// IDs from the parent's dictionaries. Each getter returns null when the parent never
        /// filled that index.
        /// </summary>
        public class AllowedCrusaders : MinAreaChange {
            int restrictionIndex;
            OnlyAllowCrusadersInfo parentChange;

            public AllowedCrusaders(OnlyAllowCrusadersInfo parentChange, int restrictionIndex) {
                this.parentChange = parentChange;
                this.restrictionIndex = restrictionIndex;
            }
            public string AllowedTags {
                get {
                    if (!parentChange.AllowedTagsByIndex.ContainsKey(restrictionIndex)) {
                        return null;
                    }
                    return parentChange.AllowedTagsByIndex[restrictionIndex];
                }
            }
            public List<int> AllowedIDs {
                get {
                    if (!parentChange.AllowedIDsByIndex.ContainsKey(restrictionIndex)) {
                        return null;
                    }
                    return parentChange.AllowedIDsByIndex[this.restrictionIndex];
                }
            }
        }

        /// <summary>
        /// Holds allowed tags and IDs per restriction index in two dictionaries, plus one
        /// AllowedCrusaders entry per area restriction that points into them.
        /// </summary>
        public class OnlyAllowCrusadersInfo : ChangeByArea<AllowedCrusaders> {
            public Dictionary<int, String> AllowedTagsByIndex = new Dictionary<int, String>();
            public Dictionary<int, List<int>> AllowedIDsByIndex = new Dictionary<int, List<int>>();

            public OnlyAllowCrusadersInfo() { }

            public OnlyAllowCrusadersInfo(string type, Dictionary<string, object> rule) {
                ReadData(type, rule);
            }

            /// <summary>
            /// Reads an optional loop point first. only_allow_crusaders stores its values at index
            /// 0 and adds one entry with no minimum, so that entry applies at every level. The
            /// by-area form stores each restrictions element at its position in the list, then adds
            /// one entry per area_restrictions element, pairing a min_area with one of those
            /// positions. Restrictions [A, B] with area_restrictions {index 1, min_area 10} and
            /// {index 0, min_area 1} give A from area 1 and B from area 10. Any other type string
            /// adds nothing.
            /// </summary>
            public void ReadData(string type, Dictionary<string, object> rule) {
                ReadLoopAt(rule);
                switch (type) {
                    case "only_allow_crusaders":
                        if (rule.ContainsKey("by_tags")) {
                            AllowedTagsByIndex.Add(0, SafeRead.GetString(rule, "by_tags"));
                        }
                        if (rule.ContainsKey("by_ids")) {
                            AllowedIDsByIndex.Add(0, SafeRead.ListInt(rule, "by_ids"));
                        }
                        AddChange(new AllowedCrusaders(this, 0));
                        break;
                    case "only_allow_crusaders_by_area":
                        var restrictions = SafeRead.ListDictStrObj(rule, "restrictions");
                        int restIndex = 0;
                        foreach (var restriction in restrictions) {
                            if (restriction.ContainsKey("by_tags")) {
                                AllowedTagsByIndex.Add(restIndex, SafeRead.GetString(restriction, "by_tags"));
                            }
                            if (restriction.ContainsKey("by_ids")) {
                                AllowedIDsByIndex.Add(restIndex, SafeRead.ListInt(restriction, "by_ids"));
                            }
                            restIndex++;
                        }
                        {
                            var areaRestrictions = SafeRead.ListDictStrObj(rule, "area_restrictions");
                            foreach (var rest in areaRestrictions) {
                                int index = SafeRead.Int(rest, "index");
                                int minArea = SafeRead.Int(rest, "min_area");
                                AllowedCrusaders ac = new AllowedCrusaders(this, index);
                                ac.MinArea = minArea;
                                this.AddChange(ac);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Sleeper rule read from sleep_heroes_by_area. It holds options shared by the whole rule
        /// plus one HeroesByArea entry per sleepers element.
        /// </summary>
        public class AreaHeroesBlocked : ChangeByArea<HeroesByArea> {
            public bool CanFieldBlockedCrusaders = true;
            public int? EffectGraphic;
            public int? FormationReplaceGraphic;
            public int? PortraitReplaceGraphic;
            public List<int> BlockedHeroFormationAbilities = new List<int>();
            public List<HeroesByArea> EffectedByArea;
            public AreaHeroesBlocked(Dictionary<string, object> data) {
                ReadLoopAt(data);
                if (data.ContainsKey("replace_with_doodad")) {
                    FormationReplaceGraphic = SafeRead.Int(data, "replace_with_doodad");
                } else {
                    FormationReplaceGraphic = null;
                }
                if (data.ContainsKey("replace_portrait_with_graphic")) {
                    PortraitReplaceGraphic = SafeRead.Int(data, "replace_portrait_with_graphic");
                } else {
                    PortraitReplaceGraphic = null;
                }
				// Without an explicit effect_graphic, the fixed default is used only when no
				// portrait replacement was given. With a portrait replacement, the effect graphic
				// is null.
				if (data.ContainsKey("effect_graphic")) {
					EffectGraphic = SafeRead.Int(data, "effect_graphic");
				} else {
					EffectGraphic = (this.PortraitReplaceGraphic == null) ? (int?)4451 : null;
				}
                if (data.ContainsKey("sleeper_formation_abilities")) {
                    BlockedHeroFormationAbilities = SafeRead.ListInt(data, "sleeper_formation_abilities");
                }
                // can_field_crusaders defaults to true when absent.
                if (data.ContainsKey("can_field_crusaders")) {
                    CanFieldBlockedCrusaders = SafeRead.Bool(data, "can_field_crusaders");
                }
                AddChanges(
                    SafeRead.ListDictStrObj(data, "sleepers").Select(
                    (dict) => new HeroesByArea(dict))
                );
            }
        }

        public class HeroesByArea : MinAreaChange, IComparable<HeroesByArea> {
            public List<int> Seats;

            /// <summary>
            /// min_area and seats are both read without a presence check.
            /// </summary>
            public HeroesByArea(Dictionary<string, object> data) {
                this.MinArea = SafeRead.Int(data, "min_area");
                this.Seats = SafeRead.ListInt(data, "seats");
            }

            /// <summary>
            /// Satisfies IComparable&lt;HeroesByArea&gt; while keeping the MinArea ordering of the
            /// base class.
            /// </summary>
            public new int CompareTo(HeroesByArea other) {
                return base.CompareTo(other);
            }
        }

		public class DifficultyAdjustmentData {
			public double Offset;
			public double GrowthMultiplier = 1.0;
			public DifficultyAdjustmentData() { }

			/// <summary>
			/// Reading replaces both values. A later difficulty_adjustment rule that omits a key
			/// resets it to its default instead of keeping the earlier value.
			/// </summary>
			public void ReadFrom(Dictionary<string, object> data) {
				if (data.ContainsKey("offset")) {
					Offset = SafeRead.Double(data, "offset");
				} else {
					Offset = 0;
				}
				if (data.ContainsKey("growth_mult")) {
					GrowthMultiplier = SafeRead.Double(data, "growth_mult");
				} else {
					GrowthMultiplier = 1.0;
				}
			}
		}


        public class SlotOffsetData : MinAreaChange {
            public Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();
            public SlotOffsetData() { }
            public SlotOffsetData(Dictionary<string, object> data) {
                AddData(data);
            }

            /// <summary>
            /// Accepts one slot_id with optional x and y that default to 0, parallel slot_ids,
            /// x_offsets and y_offsets lists, or both. The parallel lists are paired by position
            /// and cut to the shortest: three IDs with two x values and three y values give two
            /// offsets. A slot ID already in Offsets makes Dictionary.Add throw. A min_area here
            /// overwrites any earlier one.
            /// </summary>
            public void AddData(Dictionary<string, object> data) {
                if (data.ContainsKey("min_area")) {
                    this.MinArea = SafeRead.Int(data, "min_area");
                }
                if (data.ContainsKey("slot_id")) {
                    int slotID = SafeRead.Int(data, "slot_id");
                    float x = 0, y = 0;
                    if (data.ContainsKey("x")) {
                        x = (float)SafeRead.Double(data, "x");
                    }
                    if (data.ContainsKey("y")) {
                        y = (float)SafeRead.Double(data, "y");
                    }
                    this.Offsets.Add(slotID, new Vector2(x, y));
                }
                if (data.ContainsKey("slot_ids") && data.ContainsKey("x_offsets") && data.ContainsKey("y_offsets")) {
                    var slotIDs = SafeRead.ListInt(data, "slot_ids");
                    var x_offsets = SafeRead.ListDouble(data, "x_offsets");
                    var y_offsets = SafeRead.ListDouble(data, "y_offsets");
                    for (int i = 0; i < Math.Min(slotIDs.Count, Math.Min(x_offsets.Count, y_offsets.Count)); ++i) {
                        this.Offsets.Add(slotIDs[i], new Vector2((float)x_offsets[i], (float)y_offsets[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Splits offset data into area entries. Data with min_area becomes a new entry, and data
        /// without it merges into one global entry created on first use. The global entry has no
        /// minimum, so the base class scan picks it at every level once it exists.
        /// </summary>
        public class SlotOffsetSet : ChangeByArea<SlotOffsetData> {
            SlotOffsetData globalSlotOffsets;
			public SlotOffsetSet() : base() { }

			public void AddData(Dictionary<string, object> data) {
                if (data.ContainsKey("min_area")) {
                    this.AddChange(new SlotOffsetData(data));
                } else {
                    if (globalSlotOffsets == null) {
                        globalSlotOffsets = new SlotOffsetData();
                        this.AddChange(globalSlotOffsets);
                    }
                    globalSlotOffsets.AddData(data);
                }
            }
        }

        /// <summary>
        /// Fields that MonsterEffectsInfo does not set keep their defaults: null for references and
        /// nullable values, false for StartAtDeath.
        /// </summary>
        public struct MonsterEffect {
            public string EffectString;
            public int? BubbleGraphic;
            public string Targets;
            public int? PersistAfterDeathSeconds;
            public bool StartAtDeath;
            public Dictionary<string, object> Data;
        }

        /// <summary>
        /// One escort for a formation slot. In the list form of EscortInfo only one of Graphic and
        /// HeroID is set, depending on the hero flag.
        /// </summary>
        public struct SlotEscort {
            public int SlotID;
            public int? Graphic;
            public int? HeroID;
            public string Name;
            public int HP;
            public List<int> FormationAbilityIDs;
            public FormationSlot.FormationSlotSorting Sort;
        }
        /// <summary>
        /// Reads escorts in one of two forms: a single escort under slot_id, or parallel lists
        /// under slot_ids. slot_id wins when both are present. min_area is read last in either
        /// case.
        /// </summary>
        public class EscortInfo : MinAreaChange, IComparable<EscortInfo> {
            public List<SlotEscort> Escorts = new List<SlotEscort>();
			public EscortInfo(Dictionary<string, object> data) {
				if (data.ContainsKey("slot_id")) {
					SlotEscort escort = new SlotEscort();
					escort.SlotID = SafeRead.Int(data, "slot_id");
					escort.Graphic = data.ContainsKey("graphic") ? (int?)SafeRead.Int(data, "graphic") : null;
					escort.HeroID = data.ContainsKey("hero_id") ? (int?)SafeRead.Int(data, "hero_id") : null;
					escort.HP = SafeRead.Int(data, "hp");
					// IDs of -1 are dropped. If nothing is left, only the first element of
					// formation_ability_id_sets is used, and only if that element is itself a
					// list; its -1 values are dropped as well.
					escort.FormationAbilityIDs = Engine.Utilities.SafeRead.ListInt(data, "formation_ability_ids", "formation_ability_id", false).Where((id) => id != -1).ToList();
					if (escort.FormationAbilityIDs == null || escort.FormationAbilityIDs .Count == 0) {
						if (data.ContainsKey("formation_ability_id_sets")) {
							var ids = SafeRead.ListObject(data, "formation_ability_id_sets");
							if (ids.Count > 0) {
								if (ids[0] is List<object>) {
									if (escort.FormationAbilityIDs == null) {
										escort.FormationAbilityIDs = new List<int>();
									}
									foreach (var idValue in (List<object>)ids[0]) {
										int exactId = Convert.ToInt32(idValue);
										if (exactId != -1) {
											escort.FormationAbilityIDs.Add(exactId);
										}
									}
								}
							}
						}
					}
					// Single-form escorts always use the default sort position.
					escort.Name = data.ContainsKey("name") ? SafeRead.GetString(data, "name") : "an Escort";
					escort.Sort = FormationSlot.FormationSlotSorting.Default;
					Escorts.Add(escort);
				}else if(data.ContainsKey("slot_ids")) {
					var ids = SafeRead.ListInt(data, "slot_ids");
					// Each per-escort list is padded to the number of slot IDs: missing graphics
					// become -1, hero flags 0, hit points 0 and sort positions "default". Longer
					// lists keep their extra values, which the loop never reads.
					var graphics = EnsureLength(SafeRead.ListInt(data, "graphics", null, false), ids.Count, -1);
					// hero_ids holds flags, not IDs: a 1 means the same position in graphics holds
					// a hero ID. slot_ids [3, 5], graphics [7, 12] and hero_ids [0, 1] give slot 3
					// graphic 7 and slot 5 hero 12.
					var isHero = EnsureLength(SafeRead.ListInt(data, "hero_ids", null, false), ids.Count, 0).Select((isId) => isId == 1).ToList();
					var hps = EnsureLength(SafeRead.ListInt(data, "hps", null, false), ids.Count, 0);
					var sorting = EnsureLength(SafeRead.ListString(data, "sorting_positions", null, false), ids.Count, "default");

					List<List<int>> formationAbilityIDs;
					if (data.ContainsKey("formation_ability_ids")) {
						// A flat formation_ability_ids list gives each escort, by position, a
						// one-element list.
						formationAbilityIDs = SafeRead.ListInt(data, "formation_ability_ids").Select(id => id.ToSingleEnumerable().ToList()).ToList();
					} else if (data.ContainsKey("formation_ability_id_sets")) {
						formationAbilityIDs = new List<List<int>>();
						//Then we're getting a series of lists
						var listRaw = SafeRead.ListObject(data, "formation_ability_id_sets");
						foreach (var idSetRaw in listRaw) {
							List<int> idSet = new List<int>();
							// A set that is not a list becomes an empty list, so positions stay
							// aligned with slot_ids.
							if (idSetRaw is List<object>) {
								foreach (var idRaw in (List<object>)idSetRaw) {
									idSet.Add(Convert.ToInt32(idRaw));
								}
							}
							formationAbilityIDs.Add(idSet);
						}
					} else {
						formationAbilityIDs = new List<List<int>>();
					}
					// Missing sets are padded with one shared empty list. Each escort's list is
					// filtered into a new list below, so the sharing never reaches an escort.
					formationAbilityIDs = EnsureLength(formationAbilityIDs, ids.Count, new List<int>());

					var names = data.ContainsKey("names") ? SafeRead.ListString(data, "names", null, false) : new List<string>();
					names = EnsureLength(names, ids.Count, "an Escort");

					for (int escortNum = 0; escortNum < ids.Count; ++escortNum) {
						SlotEscort escort = new SlotEscort();
						escort.SlotID = ids[escortNum];
						escort.Graphic = isHero[escortNum] ? (int?)null : graphics[escortNum];
						escort.HeroID = isHero[escortNum] ? (int?)graphics[escortNum] : null;
						escort.Name = names[escortNum];
						escort.HP = hps[escortNum];
						escort.FormationAbilityIDs = formationAbilityIDs[escortNum].Where((id) => id != -1).ToList();
						// Only "top" and "bottom" are recognised. Any other value, including the
						// padding "default", gives the default sort.
						switch (sorting[escortNum]) {
							case "top": escort.Sort = FormationSlot.FormationSlotSorting.Top; break;
							case "bottom": escort.Sort = FormationSlot.FormationSlotSorting.Bottom; break;
							default: escort.Sort = FormationSlot.FormationSlotSorting.Default; break;
						}
						Escorts.Add(escort);
					}
				}
				if (data.ContainsKey("min_area")) {
					MinArea = SafeRead.Int(data, "min_area");
				}
			}

			/// <summary>
			/// Pads in place and returns the same list, or a new list when given null. It never
			/// shortens a list.
			/// </summary>
			private static List<T> EnsureLength<T>(List<T> list, int length, T fill) {
				if (list == null) list = new List<T>();
				while (list.Count < length) {
					list.Add(fill);
				}
				return list;
			}

            /// <summary>
            /// Satisfies IComparable&lt;EscortInfo&gt; with the base MinArea ordering.
            /// </summary>
            public new int CompareTo(EscortInfo info) {
                return base.CompareTo(info);
            }
        }

        public class HeroDeathWipeData : MinAreaChange {
            public List<int> SlotIDs;
            public GraphicDef KillGraphic;
            /// <summary>
            /// slot_ids wins over slot_id. With neither key, the slot list is empty rather than
            /// null, and KillGraphic is null without kill_graphic.
            /// </summary>
            public HeroDeathWipeData(Dictionary<string, object> data) {
                if (data.ContainsKey("min_area")) {
                    MinArea = SafeRead.Int(data, "min_area");
                }
                if (data.ContainsKey("slot_ids")) {
                    SlotIDs = SafeRead.ListInt(data, "slot_ids");
                } else if (data.ContainsKey("slot_id")) {
                    SlotIDs = new List<int>();
                    SlotIDs.Add(SafeRead.Int(data, "slot_id"));
                } else {
                    SlotIDs = new List<int>();
                }
                if (data.ContainsKey("kill_graphic")) {
                    string graphicName = SafeRead.GetString(data, "kill_graphic");
                    // One prefixed name is mapped to the bare name before the lookup; all other
                    // names pass through unchanged.
                    if (graphicName == "Animations.EffectExplosion") {
                        graphicName = "EffectExplosion";
                    }
                    KillGraphic = GraphicFactory.Instance.GetGraphicDefByName(graphicName);
                } else {
                    KillGraphic = null;
                }
            }
        }
		
		public class BossDropBuffData {
			public int BuffID;
			public int Every;
			/// <summary>
			/// Both values are read without presence checks.
			/// </summary>
			public BossDropBuffData(Dictionary<string, object> data) {
				BuffID = SafeRead.Int(data, "buff_id");
				Every = SafeRead.Int(data, "every");
			}
		}

		public class MonsterDropBuffData {
			public int BuffID;
			public int MonsterID;

			/// <summary>
			/// Null when if_killed_within_time is absent; otherwise stored as a float.
			/// </summary>
			public float? AllowedKillTime;

			public MonsterDropBuffData(Dictionary<string, object> data) {
				BuffID = SafeRead.Int(data, "buff_id");
				MonsterID = SafeRead.Int(data, "monster_id");
				if (data.ContainsKey("if_killed_within_time")) {
					AllowedKillTime = (float)SafeRead.Double(data, "if_killed_within_time");
				}
			}
		}

		public class MonsterEffectsInfo {
			public HashSet<int> MonsterIDs = new HashSet<int>();

			public List<MonsterEffect> Effects = new List<MonsterEffect>();

			/// <summary>
			/// Collects effects from three optional forms, all additive: one effect_string with an
			/// optional bubble_graphic, parallel effect_strings and bubble_graphics, and
			/// effect_details entries with more fields. Monster IDs come from monster_id and
			/// monster_ids together, and the set removes repeats.
			/// </summary>
			public MonsterEffectsInfo(Dictionary<string, object> data) {
				if (data.ContainsKey("monster_id")) {
					MonsterIDs.Add(SafeRead.Int(data, "monster_id"));
				}
				if (data.ContainsKey("monster_ids")) {
					MonsterIDs.AddRange(SafeRead.ListInt(data, "monster_ids"));
				}
				if (data.ContainsKey("effect_string")) {
					int? bubble = data.ContainsKey("bubble_graphic") ? (int?)SafeRead.Int(data, "bubble_graphic") : null;
					Effects.Add(new MonsterEffect() {
						EffectString = SafeRead.GetString(data, "effect_string"),
						BubbleGraphic = bubble
					});
				}
				if (data.ContainsKey("effect_strings")) {
					var strings = SafeRead.ListString(data, "effect_strings");
					// bubble_graphics may be shorter than effect_strings, and positions past its
					// end get a null bubble. Three strings with one bubble give the bubble to the
					// first effect only.
					var bubbles = data.ContainsKey("bubble_graphics") ? SafeRead.ListInt(data, "bubble_graphics") : null;
					for (int i = 0; i < strings.Count; i++) {
						Effects.Add(new MonsterEffect() {
							EffectString = strings[i],
							BubbleGraphic = (bubbles != null && bubbles.Count > i) ? (int?)bubbles[i] : null
						});
					}
				}
				if (data.ContainsKey("effect_details")) {
					var effectStringList = SafeRead.ListDictStrObj(data, "effect_details");
					foreach (var effect in effectStringList) {
						// Data stays null unless random_effects or active_graphic_id is present.
						// Only those two keys are copied, as the same object references.
						Dictionary<string, object> extraData = null;
						if (effect.ContainsKey("random_effects")) {
							if (extraData == null) extraData = new Dictionary<string, object>();
							extraData["random_effects"] = effect["random_effects"];
						}
						if (effect.ContainsKey("active_graphic_id")) {
							if (extraData == null) extraData = new Dictionary<string, object>();
							extraData["active_graphic_id"] = effect["active_graphic_id"];
						}
						MonsterEffect me = new MonsterEffect() {
							EffectString = SafeRead.GetString(effect, "effect_string"),
							BubbleGraphic = effect.ContainsKey("bubble_graphic") ? (int?)SafeRead.Int(effect, "bubble_graphic") : null,
							Targets = effect.ContainsKey("targets") ? SafeRead.GetString(effect, "targets") : null,
							PersistAfterDeathSeconds = effect.ContainsKey("persist_after_death_seconds") ? (int?)SafeRead.Int(effect, "persist_after_death_seconds") : null,
							StartAtDeath = effect.ContainsKey("start_at_death") && SafeRead.Bool(effect, "start_at_death"),
							Data = extraData
						};
						Effects.Add(me);
					}
				}
			}
		}

		public class SlotFormationAbilities {
			public int FormationAbilityID;
			public List<int> SlotIDs;
			/// <summary>
			/// Both values are read without presence checks.
			/// </summary>
			public SlotFormationAbilities(Dictionary<string, object> details) {
				this.FormationAbilityID = SafeRead.Int(details, "formation_ability_id");
				this.SlotIDs = SafeRead.ListInt(details, "slots");
			}
		}

		public class SeatFormationAbilities : MinAreaChange {
			public Dictionary<int, List<int>> FormationAbilitiesBySeat = new Dictionary<int, List<int>>();
			public Dictionary<string, List<int>> FormationAbilitiesByTags = new Dictionary<string, List<int>>();
			/// <summary>
			/// Turns a listing of abilities with their seats into a seat-to-abilities map and a
			/// tags-to-abilities map. Ability 5 with seats [1, 2] and ability 7 with seats [2] give
			/// seat 1 mapped to [5] and seat 2 mapped to [5, 7]. A tags value is used whole, as a
			/// single key.
			/// </summary>
			public SeatFormationAbilities(Dictionary<string, object> details) {
				if (details.ContainsKey("min_area")) {
					this.MinArea = SafeRead.Int(details, "min_area");
				}
				var abilities = SafeRead.ListDictStrObj(details, "seats_by_ability");
				foreach (var abilityDict in abilities) {
					int faID = SafeRead.Int(abilityDict, "ability_id");
					if (abilityDict.ContainsKey("seats")) {
						var seats = SafeRead.ListInt(abilityDict, "seats");
						foreach (var seat in seats) {
							if (!this.FormationAbilitiesBySeat.ContainsKey(seat)) {
								this.FormationAbilitiesBySeat[seat] = new List<int>();
							}
							this.FormationAbilitiesBySeat[seat].Add(faID);
						}
					}
					if (abilityDict.ContainsKey("tags")) {
						string tags = SafeRead.GetString(abilityDict, "tags");
						if (!this.FormationAbilitiesByTags.ContainsKey(tags)) {
							this.FormationAbilitiesByTags[tags] = new List<int>();
						}
						this.FormationAbilitiesByTags[tags].Add(faID);
					}
				}
			}
		}

		public class SeatFormationAbilitiesByArea : ChangeByArea<SeatFormationAbilities> {
			public string FromName;
			/// <summary>
			/// Reads the loop point, an optional display name override, then one
			/// SeatFormationAbilities entry per element of abilities.
			/// </summary>
			public SeatFormationAbilitiesByArea(Dictionary<string, object> details) {
				this.ReadLoopAt(details);
				if (details.ContainsKey("from_name_override")) {
					FromName = SafeRead.GetString(details, "from_name_override");
				}
				var abilityChanges = SafeRead.ListDictStrObj(details, "abilities");
				foreach (var ability in abilityChanges) {
					this.AddChange(new SeatFormationAbilities(ability));
				}
			}
		}

		/// <summary>
		/// Shared state of a random monster entry. Chance is its slice of the roll in
		/// GetRandomMonster. Details is the whole rule dictionary, kept by reference.
		/// </summary>
		public abstract class RandomMonsterInfoBase {
			protected readonly Dictionary<string, object> newMonsterProperties = new Dictionary<string,object>();
			public readonly double Chance;
			public readonly Dictionary<string, object> Details;

			public RandomMonsterInfoBase(double chance, Dictionary<string, object> details) {
				Chance = chance;
				Details = details;
				// Every rule key except monster_ids, monster_id, chance and type is copied, so the
				// rest of the rule goes to the created monster as properties. For a future-boss
				// rule this includes use_random_future_boss_def itself.
				foreach (var key in Details.Keys) {
					if (key != "monster_ids" && key != "monster_id" && key != "chance" && key != "type") {
						newMonsterProperties[key] = Details[key];
					}
				}
			}
			public abstract MonsterDef GetMonsterDef(CrusadersGameController controller, CrusadersGame.GameScreen.AreaLevel level);
		}

		public class RandomMonsterInfo : RandomMonsterInfoBase {
			public MonsterDef Def;
			public RandomMonsterInfo(double chance, Dictionary<string, object> details)
				: base(chance, details) {

			}

			/// <summary>
			/// Builds the monster through the area level from the copied definition and the copied
			/// rule properties.
			/// </summary>
			override public MonsterDef GetMonsterDef(CrusadersGameController controller, CrusadersGame.GameScreen.AreaLevel level) {
				MonsterDef monsterDef = level.CreateMonsterDef(Def, newMonsterProperties);
				return monsterDef;
			}
		}

		public class FutureBossRandomMonsterInfo : RandomMonsterInfoBase {
			public int MinRange;
			public int MaxRange;

			public FutureBossRandomMonsterInfo(double chance, Dictionary<string, object> details)
				: base(chance, details) {

			}

			/// <summary>
			/// Collects candidate levels in steps of 5, starting at MinRange past the next multiple
			/// of 5 above the level. It then picks one candidate with the roll and takes that
			/// area's last boss. At level 23 with MinRange 0 and MaxRange 15, 23 % 5 is 3, so i =
			/// 0, 5, 10 give 25, 30 and 35. At level 25 the offset is 5, so the first candidate is
			/// 30. When MaxRange is not above MinRange the list is empty and picking from it
			/// throws.
			/// </summary>
			override public MonsterDef GetMonsterDef(CrusadersGameController controller, CrusadersGame.GameScreen.AreaLevel level) {
				List<int> possibleAreaLevels = new List<int>();
				int modResult = (level.Level % 5);
				for (int i = 0; i < MaxRange - MinRange; i += 5) {
					int areaLevel = level.Level + MinRange + i + (5 - modResult);
					possibleAreaLevels.Add(areaLevel);
				}
				int chosenAreaLevel = possibleAreaLevels[(int)Math.Floor(Engine.Utilities.Utils.RandomDouble() * possibleAreaLevels.Count)];
				var returnDef = controller.UserData.ObjectiveHandler.CurrentCampaign.GetAreaByLevel(controller.ActiveCampaignData, chosenAreaLevel).GetLastBossMonster(newMonsterProperties);

				return returnDef;
			}
		}

		public class GoldBonusAdjustment {
			public enum AdjustmentType {
				Set,
				Multiplier,
				Divisor
			}

			public AdjustmentType Type = AdjustmentType.Multiplier;
			public double Value = 1;

			/// <summary>
			/// Keys are checked in the order set, multiplier, divisor, and each key found
			/// overwrites the previous one. So divisor beats multiplier and multiplier beats set.
			/// With none of them, the adjustment stays a multiplier of 1.
			/// </summary>
			public GoldBonusAdjustment(Dictionary<string, object> details) {
				if (details.ContainsKey("set")) {
					Type = AdjustmentType.Set;
					Value = SafeRead.Double(details, "set");
				}
				if (details.ContainsKey("multiplier")) {
					Type = AdjustmentType.Multiplier;
					Value = SafeRead.Double(details, "multiplier");
				}
				if (details.ContainsKey("divisor")) {
					Type = AdjustmentType.Divisor;
					Value = SafeRead.Double(details, "divisor");
				}
			}
		}

		/// <summary>
		/// Sets the formation overlay tint by area. Optionally, it cuts the overlay away from slots
		/// whose hero has given formation abilities or their effects. ApplyEffects must run before
		/// HandleAreaChanged or RemoveEffects, since both use the controller it stores.
		/// </summary>
		public class DarkenByArea : IManualActiveGameChange, IActiveGameChange {

			int startArea;
			int everyAreas;
			double baseAmount;
			double growthAmount;
			double maxValue;
			List<int> exceptWithFAEffect = new List<int>();
			List<int> exceptWithFA = new List<int>();
			HashSet<FormationSlot> cutouts = new HashSet<FormationSlot>();
			CrusadersGame.GameScreen.CrusadersGameController controller;

			public DarkenByArea() { }


			public void InitByArea(Dictionary<string, object> details) {
				startArea = SafeRead.Int(details, "start_area");
				everyAreas = SafeRead.Int(details, "every_areas");
				baseAmount = SafeRead.Double(details, "base");
				growthAmount = SafeRead.Double(details, "growth");
				maxValue = SafeRead.Double(details, "max_value");
				InitGeneric(details);
			}

			/// <summary>
			/// Fixed setting with base 80, no growth and max 80, so HandleAreaChanged always sets a
			/// tint of 0.8.
			/// </summary>
			public void InitStatic(Dictionary<string, object> details) {
				startArea = 1;
				everyAreas = 100;
				baseAmount = 80;
				growthAmount = 0;
				maxValue = 80;
				InitGeneric(details);
			}

			/// <summary>
			/// Both exception lists stay empty unless except_slots holds them. With both empty, no
			/// slot events are hooked.
			/// </summary>
			private void InitGeneric(Dictionary<string, object> details) {
				if (details.ContainsKey("except_slots")) {
					Dictionary<string, object> exceptSlots = SafeRead.DictStrObj(details, "except_slots");

					if (exceptSlots.ContainsKey("has_fa_effect")) {
						exceptWithFAEffect = SafeRead.ListInt(exceptSlots, "has_fa_effect");
					}
					if (exceptSlots.ContainsKey("has_fa")) {
						exceptWithFA = SafeRead.ListInt(exceptSlots, "has_fa");
					}
				}
			}

			#region IManualActiveGameChange implementation

			public void ApplyEffects(CrusadersGameController controller) {
				this.controller = controller;

				// Hooks are added only when an exception list is non-empty. RemoveEffects unhooks
				// under the same test, so the lists must not change in between.
				if (this.exceptWithFAEffect.Count > 0 || this.exceptWithFA.Count > 0) {
					foreach (FormationSlot slot in controller.Formation.Slots) {
						slot.OnAddEffectBubble += BubbleChanged;
						slot.OnRemoveEffectBubble += BubbleChanged;
						slot.OnSlotHeroChange += HeroChanged;
					}
				}
			}

			private void HeroChanged(CrusadersGame.GameScreen.FormationSlot slot) {
				this.RecheckCutouts();
			}

			private void BubbleChanged() {
				this.RecheckCutouts();
			}

			/// <summary>
			/// A slot is lit when its hero has effects from any listed ability or has any listed
			/// ability active; an empty slot is never lit. The cutout set is pushed to the
			/// formation only when some slot changed state.
			/// </summary>
			private void RecheckCutouts() {
				bool differences = false;
				foreach (FormationSlot slot in controller.Formation.Slots) {
					bool slotIsLit = false;
					if (slot.HasHero) {
						foreach (int faID in this.exceptWithFAEffect) {
							if (slot.GetHero().GetEffectsByFormationAbility(faID).Any()) {
								slotIsLit = true;
								break;
							}
						}
						if (!slotIsLit) {
							foreach (int faID in this.exceptWithFA) {
								if (slot.GetHero().ActiveFormationAbilities.Any((FormationAbility fa) => fa.Def.ID == faID)) {
									slotIsLit = true;
									break;
								}
							}
						}
					}
					if (slotIsLit != this.cutouts.Contains(slot)) {
						differences = true;
						if (slotIsLit) {
							this.cutouts.Add(slot);
						} else {
							this.cutouts.Remove(slot);
						}
					}
				}
				if (differences) {
					this.controller.Formation.SetOverlayCutoutSlots(this.cutouts);
				}
			}

			/// <summary>
			/// Clears the cutouts and sets this owner's tint to 0 before unhooking slot events.
			/// </summary>
			public void RemoveEffects() {
				this.cutouts.Clear();
				this.controller.Formation.SetOverlayCutoutSlots(Enumerable.Empty<FormationSlot>());
				this.controller.Formation.SetOverlayTint(this, 0.0);
				if (this.exceptWithFAEffect.Count > 0 || this.exceptWithFA.Count > 0) {
					foreach (FormationSlot slot in controller.Formation.Slots) {
						slot.OnAddEffectBubble -= BubbleChanged;
						slot.OnRemoveEffectBubble -= BubbleChanged;
						slot.OnSlotHeroChange -= HeroChanged;
					}
				}
			}

			/// <summary>
			/// Uses the controller's current area level, not the argument. With start 10, every 5,
			/// base 20, growth 10, max 60 and current level 27: floor(17 / 5) = 3 and 20 + 30 = 50,
			/// under the cap of 60, so the tint is 0.5. Levels before the start give a negative
			/// step count and a value below base: level 5 gives 10.
			/// </summary>
			public void HandleAreaChanged(int areaLevel) {
				double amount = (Math.Min(maxValue, baseAmount + Math.Floor((double)(this.controller.ActiveCampaignData.CurrentAreaLevel - this.startArea) / (double)this.everyAreas) * growthAmount)) / 100.0;
				this.controller.Formation.SetOverlayTint(this, amount);
			}

			#endregion

		}

		public class ReduceCrusaderLevelsByAreaInfo {
			public int Amount;
			public int StartArea;
			public int EveryAreas;

			public ReduceCrusaderLevelsByAreaInfo(Dictionary<string, object> details) {
				Amount = SafeRead.Int(details, "reduce_amount");
				StartArea = SafeRead.Int(details, "start_area");
				EveryAreas = SafeRead.Int(details, "every_areas");
			}

			/// <summary>
			/// The step count is floor((level - start) / every) + 1, raised to at least 0, then
			/// multiplied by Amount. With start 10, every 5 and amount 2: level 9 gives 0, levels
			/// 10 to 14 give 2, and level 15 gives 4.
			/// </summary>
			public int CalculateRemovedLevels(int areaLevel) {
				return (int)Math.Max(0d, Math.Floor((double)(areaLevel - StartArea) / (double)EveryAreas) + 1d) * Amount;
			}
		}

		public class RandomMonsterWaveInfo {
			public double Chance;
			public Engine.Utilities.Pair<int, int> NumRange;
			public bool ReplaceWave;
			public List<int> MonsterIDs = new List<int>();
			public Dictionary<string, object> Properties = new Dictionary<string, object>();
			public bool UniformDistribution = true;
			public double WaveDelay = 1.8;
			GameRules rules;

			public RandomMonsterWaveInfo(GameRules rules, Dictionary<string, object> details = null) {
				this.rules = rules;
				if (details != null) {
					ReadFrom(details);
				}
			}

			private void ReadFrom(Dictionary<string, object> details) {
				MonsterIDs = SafeRead.ListInt(details, "monster_ids");
				// The chance is given as a percentage and stored as a fraction, so 25 becomes
				// 0.25.
				Chance = SafeRead.Double(details, "chance") / 100.0;
				if (details.ContainsKey("monster_properties")) {
					Properties = SafeRead.DictStrObj(details, "monster_properties");
				}
				// range must be two comma-separated integers. int.Parse throws on anything else in
				// those two parts, and a string without exactly one comma falls back to 1 to 4.
				string range = SafeRead.GetString(details, "range");
				string[] rangeParts = range.Split(',');
				if (rangeParts.Length == 2) {
					NumRange = new Engine.Utilities.Pair<int, int>(int.Parse(rangeParts[0]), int.Parse(rangeParts[1]));
				} else {
					NumRange = new Engine.Utilities.Pair<int, int>(1, 4);
				}
				// replace_wave and uniform_distribution default to true when absent.
				ReplaceWave = !details.ContainsKey("replace_wave") || SafeRead.Bool(details, "replace_wave");
				UniformDistribution = !details.ContainsKey("uniform_distribution") || SafeRead.Bool(details, "uniform_distribution");
				if (details.ContainsKey("wave_delay")) {
					WaveDelay = SafeRead.Double(details, "wave_delay");
				}
			}

			/// <summary>
			/// Picks a count, then picks that many IDs from MonsterIDs with the roll, repeats
			/// allowed. Each monster is built through the area level with the shared Properties. A
			/// count above 0 needs a non-empty MonsterIDs.
			/// </summary>
			public List<MonsterDef> GetMonstersForWave(CrusadersGame.GameScreen.AreaLevel level) {
				List<MonsterDef> monsters = new List<MonsterDef>();
				int count = 0;
				if (UniformDistribution) {
					// Uniform case: range 2 to 4 gives 2 plus floor(roll × 3). For a roll in [0,
					// 1), each of 2, 3 and 4 gets a third of the roll.
					count = NumRange.First + (int)Math.Floor(Engine.Utilities.Utils.RandomDouble() * (NumRange.Second - NumRange.First + 1));
				} else {
					// Otherwise the count is 1 plus the absolute value of a standard normal draw,
					// both scaled by EnemyMultiplier and rounded. The result is then clamped to
					// the range, also scaled and rounded. With multiplier 2, range 1 to 4 and draw
					// 0.7: 2 + 1.4 = 3.4 rounds to 3, which lies inside 2 to 8.
					double mean = 1;
					double deviation = Math.Abs(Engine.Utilities.Utils.BoxMullerRandomNormal(0, 1));
					double multiplier = rules.EnemyMultiplier;
					mean *= multiplier;
					deviation *= multiplier;
					int min = (int)Math.Round(NumRange.First * multiplier);
					int max = (int)Math.Round(NumRange.Second * multiplier);
					count = (int)Math.Round(mean + deviation);
					count = Math.Max(min, count);
					count = Math.Min(max, count);
				}
				for (int i = 0; i < count; i++) {
					int monsterID = MonsterIDs[(int)Math.Floor(Engine.Utilities.Utils.RandomDouble() * MonsterIDs.Count)];
					monsters.Add(level.CreateMonsterDef(monsterID, Properties));
				}
				return monsters;
			}
		}
	}
}
